using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Unicode;

namespace Valberix.Core.Members;

/// <summary>
/// The decoded body of a network message, read from the raw bytes the
/// wire handed us. Strict UTF-8 is proven first, so bytes that don't
/// decode are refused outright.
/// The document is parsed once, when bytes come in, with a nesting
/// bound, so a body built to exhaust the parser's stack is refused.
/// Named fields are read on demand from that parsed form.
/// </summary>
public sealed class SharedLinkMessage
{
    /// <summary>
    /// Holds either a cloned root or an element inside that clone, so it stays readable after the
    /// parsed document is disposed.
    /// </summary>
    private readonly JsonElement fields;

    private SharedLinkMessage(JsonElement fields)
    {
        this.fields = fields;
    }

    public static SharedLinkMessage? Parse(ReadOnlySpan<byte> json)
    {
        // Trailing spaces are dropped before anything is checked.
        var length = json.Length;
        // Only 0x20 is trimmed; tabs, carriage returns and line feeds stay and are left for the
        // parser to judge.
        while (length > 0 && json[length - 1] == 0x20)
        {
            length--;
        }

        var whole = json[..length];

        // A JSON text has to be UTF-8, so bytes that don't decode are
        // refused outright.
        if (SharedLinkWire.TooDeep(whole) || !Utf8.IsValid(whole))
        {
            return null;
        }

        // The copy holds the raw body, so on the way out it is zeroed.
        var sheet = whole.ToArray();

        try
        {
            // Nesting past 32 makes the parser throw JsonException, which the catch below turns
            // into null.
            using var document = JsonDocument.Parse(sheet, new JsonDocumentOptions { MaxDepth = SharedLinkWire.DepthMost });
            // Clone is needed because the document is disposed when the using ends, which would
            // leave RootElement unreadable. An array, string or other non-object root gives null.
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? new SharedLinkMessage(document.RootElement.Clone())
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sheet);
        }
    }

    /// <summary>
    /// Absent, non-string and undecodable values all read as null, so callers can't tell them
    /// apart.
    /// </summary>
    public string? Text(string key) =>
        fields.TryGetProperty(key, out var value) ? TextOf(value) : null;

    public long? Whole(string key)
    {
        // Only 0 through 2^53 − 1 comes back. "1.0", "1e3" and negatives give null, as does
        // 9007199254740992.
        if (!fields.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        // A fraction or an exponent spelling is not a whole, even when its value is.
        if (value.GetRawText().AsSpan().IndexOfAny(['.', 'e', 'E']) >= 0 || !value.TryGetInt64(out var whole))
        {
            return null;
        }

        // The largest whole a double holds exactly.
        return whole is < 0 or > 9007199254740991 ? null : whole;
    }

    /// <summary>
    /// Only JSON true or false; the string "true" gives null.
    /// </summary>
    public bool? Flag(string key) =>
        fields.TryGetProperty(key, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    /// <summary>
    /// The child shares this message's element; nothing is reparsed.
    /// </summary>
    public SharedLinkMessage? Object(string key) =>
        fields.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Object
            ? new SharedLinkMessage(value)
            : null;

    public IReadOnlyList<SharedLinkMessage>? Objects(string key)
    {
        if (!fields.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // Entries that aren't objects are dropped, so the list can be shorter than the array.
        // Compare it with Count to catch that.
        return value.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.Object)
            .Select(item => new SharedLinkMessage(item))
            .ToList();
    }

    public IReadOnlyList<string>? Texts(string key)
    {
        if (!fields.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // Items that aren't strings are dropped the same way.
        return value.EnumerateArray().Select(TextOf).OfType<string>().ToList();
    }

    public int? Count(string key) =>
        fields.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.GetArrayLength()
            : null;

    /// <summary>
    /// True even when the value is JSON null; IsNull tells the two apart.
    /// </summary>
    public bool Has(string key) => fields.TryGetProperty(key, out _);

    public bool IsNull(string key) =>
        fields.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Null;

    public override string ToString() => fields.GetRawText();

    private static string? TextOf(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        try
        {
            return value.GetString();
        }
        catch (InvalidOperationException)
        {
            // A value that can't be made into a string reads as absent.
            return null;
        }
    }
}
