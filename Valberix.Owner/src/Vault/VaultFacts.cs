using System.Text.Json;

namespace Valberix.Owner.Vault;

/// <summary>
/// Failed attempts at one step: retried once Wait seconds have passed since the last failure,
/// given up after Most failures.
/// </summary>
public sealed record VaultTries(int Failures, double Last, string Reason)
{
    public const double Wait = 600;
    public const int Most = 6;

    public bool GivenUp => Failures >= Most;
    /// <summary>
    /// With Last = 1000, the step is due from now = 1600 on, and never once six failures are
    /// recorded.
    /// </summary>
    public bool IsDue(double now) => !GivenUp && now - Last >= Wait;

    /// <summary>
    /// A null earlier starts the count at one; time and reason are always replaced.
    /// </summary>
    public static VaultTries Failed(VaultTries? earlier, double now, string reason)
        => new((earlier?.Failures ?? 0) + 1, now, reason);
}

/// <summary>Everything the tabs read, completed from disk. Defaults are as if nothing has run.</summary>
public sealed record VaultFacts
{
    public required bool KeyHeld { get; init; }
    public required string Pin { get; init; }
    public required bool HubOnRecord { get; init; }

    /// <summary>A different roster already holds this hub.</summary>
    public bool OtherOwner { get; init; }

    /// <summary>The key pin is on this hub under another PC's ledger (PC row lost).</summary>
    public bool KeyOtherPc { get; init; }

    public string? ConfirmedRecovery { get; init; }
    public IReadOnlyDictionary<string, string> ConfirmedPins { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, double> SignedAt { get; init; } = new Dictionary<string, double>();

    public VaultTries? Install { get; init; }
    public VaultTries? Recovery { get; init; }
    public IReadOnlyDictionary<string, VaultTries> Servers { get; init; } = new Dictionary<string, VaultTries>();
    public VaultTries? Update { get; init; }

    public IReadOnlySet<string> Removed { get; init; } = new HashSet<string>();

    /// <summary>
    /// The recovery-installed.json row names the hub's revocation list too. Legacy one-line
    /// sentences predate it; their listing is then still read, but nothing is purged on that
    /// basis.
    /// </summary>
    public bool RemovedKnown { get; init; } = true;
    public bool UpdateKnown { get; init; } = true;

    public required double Now { get; init; }
}

/// <summary>Reads that cost nothing when the value is not there or not the kind asked for.</summary>
internal static class Lossy
{
    /// <summary>
    /// A JSON null reads the same as a missing field, and a non-object value never has fields.
    /// </summary>
    public static JsonElement? Field(JsonElement value, string name)
        => value.ValueKind == JsonValueKind.Object
           && value.TryGetProperty(name, out var field)
           && field.ValueKind != JsonValueKind.Null
            ? field : null;

    public static string? Text(JsonElement value, string name)
        => Field(value, name) is { ValueKind: JsonValueKind.String } f ? f.GetString() : null;

    /// <summary>
    /// Only a literal true counts; "true" or 1 reads as false.
    /// </summary>
    public static bool True(JsonElement value, string name)
        => Field(value, name) is { ValueKind: JsonValueKind.True };

    public static long? Whole(JsonElement value, string name)
    {
        if (Field(value, name) is not { ValueKind: JsonValueKind.Number } f) return null;
        if (f.TryGetInt64(out var whole)) return whole;
        // Integral numbers that TryGetInt64 rejects, such as 3.0 or 1e3, still count. The upper
        // bound is strict because long.MaxValue as a double rounds up to 2^63, which would
        // overflow the cast, while long.MinValue is exactly -2^63.
        if (f.TryGetDouble(out var real) && real == Math.Floor(real)
            && real >= long.MinValue && real < long.MaxValue)
            return (long)real;
        return null;
    }

    public static double? Number(JsonElement value, string name)
        => Field(value, name) is { ValueKind: JsonValueKind.Number } f && f.TryGetDouble(out var real) ? real : null;

    /// <summary>An array of plain strings; anything else inside voids the whole thing.</summary>
    public static List<string>? Texts(JsonElement value, string name)
    {
        if (Field(value, name) is not { ValueKind: JsonValueKind.Array } array) return null;
        var list = new List<string>();
        foreach (var item in array.EnumerateArray())
        {
            // One non-string item voids the list, but an empty array gives an empty list rather
            // than null.
            if (item.ValueKind != JsonValueKind.String) return null;
            list.Add(item.GetString()!);
        }
        return list;
    }

    /// <summary>
    /// An absent or null field counts as fitting; only a present field of another kind fails.
    /// </summary>
    public static bool Fits(JsonElement value, string name, JsonValueKind kind)
        => Field(value, name) is { } field ? field.ValueKind == kind : true;

    public static string? Recipient(JsonElement value, string name)
    {
        var text = Text(value, name);
        // The text is kept only when AgeSeal.PublicKeyOf returns non-null for it.
        return text is not null && AgeSeal.PublicKeyOf(text) is not null ? text : null;
    }
}
