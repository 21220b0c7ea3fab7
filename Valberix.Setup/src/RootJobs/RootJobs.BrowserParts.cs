using System.Text.Json;

namespace Valberix.Setup.RootJobs;

/// <summary>The keys a browser job's reply may carry, read from its probe. <see cref="Files"/>
/// is the files it laid down, and <see cref="VerifiedScreens"/> is each screen it verified.</summary>
/// <remarks>An absent key reads as null, with four exceptions: <see cref="Missing"/> reads as
/// empty, <see cref="Added"/> as false, and <see cref="Files"/> and
/// <see cref="VerifiedScreens"/> as empty maps.</remarks>
public sealed record BrowserParts(string? State, IReadOnlyList<string>? Missing,
    IReadOnlyDictionary<string, string?>? Files, string? Unit, IReadOnlyList<BrowserPorts>? Ports,
    bool Added, long? Broker, long? Worker, bool? ProofKept,
    IReadOnlyDictionary<string, long>? VerifiedScreens)
{
    /// <summary>The given probe, turned into its parts. Null means nothing was given at all.</summary>
    public static BrowserParts? Read(JsonElement? value)
    {
        // A missing probe, an undefined element and a JSON null all mean that nothing was given.
        if (value is null || value.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;
        var given = value.Value;

        JsonElement? Member(string name) => RootServer.Member(given, name);
        // Missing falls back to an empty list, both when the key is absent and when one entry is
        // not text. Added falls back to false, while ProofKept stays null so that an absent flag
        // differs from false.
        return new BrowserParts(
            Text(Member("state")),
            Strings(Member("missing")) ?? [],
            Files: FilesOf(Member("files")),
            Unit: Text(Member("unit")),
            Ports: PortsOf(Member("ports")),
            Added: Flag(Member("added")) ?? false,
            Broker: Whole(Member("broker")),
            Worker: Whole(Member("worker")),
            ProofKept: Flag(Member("proof_kept")),
            VerifiedScreens: ScreensOf(Member("verified_screens")));
    }

    /// <summary>The text value, this reply's way of saying a field exists at all (null when
    /// it does not).</summary>
    internal static string? Text(JsonElement? value) =>
        value is { ValueKind: JsonValueKind.String } given ? given.GetString() : null;

    /// <summary>The whole number value — an integer-valued number, never a fractional one —
    /// this reply's way of saying a count or id exists at all (null when it does not).</summary>
    internal static long? Whole(JsonElement? value) =>
        value is { ValueKind: JsonValueKind.Number } given && given.TryGetInt64(out var whole) ? whole : null;

    /// <summary>The true/false value, this reply's way of saying a field exists at all (null
    /// when it does not).</summary>
    private static bool? Flag(JsonElement? value) =>
        value is { ValueKind: JsonValueKind.True or JsonValueKind.False } given ? given.GetBoolean() : null;

    /// <summary>Each verified screen and the number it proved. The map is empty when the key is
    /// absent, and also when any one entry is not a whole number.</summary>
    private static Dictionary<string, long> ScreensOf(JsonElement? value)
    {
        // Keys compare ordinally, so screen names that differ only in case stay separate.
        var verified = new Dictionary<string, long>(StringComparer.Ordinal);
        if (value is { ValueKind: JsonValueKind.Object } given)
            foreach (var entry in given.EnumerateObject())
            {
                var Path = Whole(entry.Value);
                // One entry that is not an integer, such as 2.5 or a value beyond the long range,
                // empties the whole map and drops the entries already read.
                if (Path is not { } path) return [];
                // A repeated name keeps its last value.
                verified[entry.Name] = path;
            }
        return verified;
    }

    /// <summary>A string array, entry by entry — null (the whole array, not some of it)
    /// the moment one entry is not a string, so a half-truthful array can never be returned as
    /// though it were whole.</summary>
    private static IReadOnlyList<string>? Strings(JsonElement? value)
    {
        if (value is not { ValueKind: JsonValueKind.Array } given) return null;
        var items = new List<string>();
        foreach (var entry in given.EnumerateArray())
        {
            // One non-text entry voids the list, and Read then turns it into an empty list.
            if (entry.ValueKind != JsonValueKind.String) return null;
            // GetString does not return null for a string-kind element.
            items.Add(entry.GetString()!);
        }
        return items;
    }

    /// <summary>The reply's own file names and their text values, read from its `files`
    /// object. Null entries are skipped.</summary>
    private static Dictionary<string, string?> FilesOf(JsonElement? value)
    {
        var files = new Dictionary<string, string?>(StringComparer.Ordinal);
        if (value is not { ValueKind: JsonValueKind.Object } given) return files;
        foreach (var entry in given.EnumerateObject())
        {
            // A null value leaves the name out rather than storing null text.
            if (entry.Value.ValueKind is JsonValueKind.Null) continue;
            // Reading stops at the first value that is neither null nor text. Names before it are
            // kept, and it and everything after it are dropped.
            if (entry.Value.ValueKind is not JsonValueKind.String) return files;
            // A repeated name keeps its last text.
            files[entry.Name] = entry.Value.GetString();
        }
        return files;
    }

    /// <summary>The display list, entry by entry. The whole array is null (not just some of
    /// it) the moment one entry is not exactly a user name plus both ports: `user` must be
    /// text, and `devtools` and `screen` must be whole integers.</summary>
    private static List<BrowserPorts>? PortsOf(JsonElement? value)
    {
        if (value is not { ValueKind: JsonValueKind.Array } given) return null;
        var rows = new List<BrowserPorts>();
        foreach (var entry in given.EnumerateArray())
        {
            // A row is added only once all three members have been read, and any failed entry
            // voids the whole list.
            if (Text(RootServer.Member(entry, "user")) is not { } user) return null;
            if (Whole(RootServer.Member(entry, "devtools")) is not { } devtools) return null;
            if (Whole(RootServer.Member(entry, "screen")) is not { } screen) return null;
            rows.Add(new BrowserPorts(user, devtools, screen));
        }
        return rows;
    }
}
