/*
 * Tracks one device's attempt to join a shared link by code, and derives the values that attempt
 * sends and checks. SharedLinkJoinValues turns the code into a lookup string and a code key, seals
 * the hello under the code key, and opens replies with it. It also hashes an offer into the
 * transcript that yields the link key. SharedLinkJoinCode holds per-code state across tries:
 * NewTry installs a fresh pair, End and LinkGone close the try, and Hold pushes back the next
 * find.
 */
using System.Security.Cryptography;
using System.Text;

namespace Valberix.Core.Members;

public sealed record SharedLinkCodeState(
    SharedLinkCodeStage Stage,
    Guid? Link = null,
    SharedLinkCodeLine? Line = null);

/// <summary>
/// A decoded reply to a code: an offer to accept, or a refusal where Busy is true for "busy" and
/// false for "ended".
/// </summary>
public abstract record SharedLinkCodeRead
{
    public sealed record Offered(SharedLinkOffer Offer) : SharedLinkCodeRead;

    public sealed record Full(bool Busy) : SharedLinkCodeRead;
}

public sealed record SharedLinkCodeLine(SharedLinkCodeLineKind Kind, string? From = null)
{
    /// <summary>
    /// End checks the Kind, not the instance, so any line of the same kind behaves the same.
    /// </summary>
    public static readonly SharedLinkCodeLine NotNow =
        new(SharedLinkCodeLineKind.NotNow);

    public static readonly SharedLinkCodeLine Again =
        new(SharedLinkCodeLineKind.Again);
}

internal sealed class SharedLinkJoinCode(string lookup, string code)
{
    public string Lookup => lookup;

    public string Code => code;

    public SharedLinkJoinStep Step { get; set; }

    // The key pair; null once the try ends.
    public byte[]? D { get; set; }

    public byte[]? RD { get; set; }

    public string? Box { get; set; }

    // The unopened offer and the link it names, while being accepted.
    public byte[]? Offer { get; set; }

    public Guid? Link { get; set; }

    // The first poll that found the code. Null before the first one.
    public DateTimeOffset? FirstFind { get; set; }

    public DateTimeOffset TryFind { get; set; }

    public DateTimeOffset? EndedAt { get; set; }

    public List<Guid> Numbered { get; set; } = [];

    public int Hellos { get; set; }

    public DateTimeOffset? LastHello { get; set; }

    public DateTimeOffset? FindAfter { get; set; }

    public bool HeldLong { get; set; }

    public SharedLinkCodeLine? Line { get; set; }

    public List<SharedLinkJoinTry> Tries { get; set; } = [];

    /// <summary>
    /// With a first find, kept for CountLife from that poll; otherwise for TryLife from the end, or
    /// from the try start while no end is set.
    /// </summary>
    public DateTimeOffset KeptUntil =>
        FirstFind is { } first ? first + SharedLinkJoins.CountLife
        : (EndedAt ?? TryFind) + SharedLinkJoins.TryLife;

    public bool Refused => Line?.Kind == SharedLinkCodeLineKind.Refused;

    /// <summary>
    /// After 1 hello the wait is HelloGaps[0], after 2 it is HelloGaps[1], and past HellosMost it
    /// stays on HelloGaps[HellosMost - 1]. MinValue means no hello yet, so one is due at once.
    /// </summary>
    public DateTimeOffset HelloAt => LastHello is { } last && Hellos > 0 ?
        last + SharedLinkJoins.HelloGaps[Math.Min(Hellos, SharedLinkJoins.HellosMost) - 1]
        : DateTimeOffset.MinValue;

    public void End(SharedLinkCodeLine? line, DateTimeOffset now, bool keepPair = false)
    {
        Step = SharedLinkJoinStep.Ended;
        EndedAt = now;
        // Checking numbers for three counting times says not now.
        Line = line?.Kind == SharedLinkCodeLineKind.Again && Numbered.Count >= 3 ?
            SharedLinkCodeLine.NotNow : line;
        // With keepPair, D, RD and Offer stay set and unzeroed.
        if (!keepPair) DropPair();
    }

    public void DropPair()
    {
        // Each array is zeroed in place before its reference is cleared.
        foreach (var key in new[] { D, RD, Offer })
        {
            if (key is not null)
                CryptographicOperations.ZeroMemory(key);
        }
        D = RD = Offer = null;
    }

    public void LinkGone(DateTimeOffset now)
    {
        // Only a linked try ends here, with no line; any other step is left as it is.
        if (Step == SharedLinkJoinStep.Linked)
            End(null, now);
    }

    public void NewTry(byte[] d, byte[] rD, DateTimeOffset now,
        DateTimeOffset? tryFind = null)
    {
        DropPair();
        Step = SharedLinkJoinStep.Finding;
        D = d; RD = rD;
        Link = null; Box = null;
        // tryFind sets the try's start to a given time instead of now, which KeptUntil uses while
        // FirstFind is null.
        TryFind = tryFind ?? now;
        EndedAt = null;
        Hellos = 0; LastHello = null; Line = null;
        // A hold still in the future survives the new try; only an expired or absent one is
        // cleared.
        if (FindAfter is null || FindAfter <= now)
        {
            FindAfter = null;
            HeldLong = false;
        }
    }

    public void Hold(DateTimeOffset until, bool held)
    {
        // A hold only moves later: an earlier until is ignored, while an equal one still replaces
        // HeldLong.
        if (FindAfter is { } current && current > until) return;
        FindAfter = until;
        HeldLong = held;
    }

    public override string ToString() =>
        $"SharedLinkJoinCode(lookup: {Lookup}, step: {Step}, " +
        $"pair: {(D is null ? "none" : "kept")}, " +
        $"offer: {(Offer is null ? "none" : "kept")}, " +
        $"link: {Link?.ToString("D") ?? "none"}, numbers: {Numbered.Count}, " +
        $"hellos: {Hellos}, line: {Line?.Kind.ToString() ?? "none"})";
}

// One entry in a code's try list, one per link the device has had under
// the code.
internal sealed class SharedLinkJoinTry
{
    public SharedLinkJoinTry(Guid link) => Link = link;

    public Guid Link { get; set; }

    public bool Pressed { get; set; }

    public string? Value { get; set; }

    public string? Name { get; set; }

    public SharedLinkCause? Cause { get; set; }

    public bool Gone { get; set; }

    public bool CodeKept { get; set; } = true;

    public bool Waits => Cause == SharedLinkCause.Time && CodeKept;

    public void Unpress()
    {
        Pressed = false;
        Value = Name = null;
    }

    public override string ToString() =>
        $"SharedLinkJoinTry(link: {Link:D}, pressed: {Pressed}, " +
        $"value: {(Value is null ? "none" : "kept")}, " +
        $"cause: {Cause?.ToString() ?? "none"}, gone: {Gone})";
}

public static class SharedLinkJoinValues
{
    /// <summary>
    /// Compared ordinally, so case must match: "Mac" is not a kind.
    /// </summary>
    public static readonly IReadOnlySet<string> Kinds = new HashSet<string>(
        ["mac", "iphone", "pc", "android"], StringComparer.Ordinal);

    /// <summary>
    /// ASCII encoding turns each non-ASCII character into '?', so codes differing only there hash
    /// alike.
    /// </summary>
    public static byte[] Cs(string code) =>
        SHA256.HashData(Join("code", Encoding.ASCII.GetBytes(code)));

    /// <summary>
    /// Lookup and CodeKey use the same Cs and code bytes but different label words, giving separate
    /// derivations.
    /// </summary>
    public static string Lookup(string code) =>
        SharedLinkWire.Hex(SharedLinkWire.Hkdf(
            Cs(code), Encoding.ASCII.GetBytes(code), Join("lookup"), 16));

    public static byte[] CodeKey(string code) =>
        SharedLinkWire.Hkdf(Cs(code), Encoding.ASCII.GetBytes(code), Join("code key"), 32);

    public static byte[] Commit(byte[] deviceKey, byte[] rD) =>
        SHA256.HashData(Join("commit", deviceKey, rD));

    public static string HelloJson(byte[] deviceKey, byte[] commit, string kind) =>
        SharedLinkJson.Object([
            ("t", SharedLinkJson.Text("hello")),
            ("key", SharedLinkJson.Text(SharedLinkWire.B64u(deviceKey))),
            ("commit", SharedLinkJson.Text(SharedLinkWire.B64u(commit))),
            ("kind", SharedLinkJson.Text(kind))]).Written;

    public static byte[] Hello(string code, byte[] deviceKey,
        byte[] commit, string kind) =>
        SharedLinkWire.Seal(CodeKey(code), HelloJson(deviceKey, commit, kind));

    // Trailing spaces are padding and are not hashed.
    public static byte[] OfferHash(byte[] bytes)
    {
        // Example: "ab" plus two spaces hashes as "ab"; an all-space offer hashes as empty input.
        var length = bytes.Length;
        while (length > 0 && bytes[length - 1] == (byte)' ') length--;
        return SHA256.HashData(bytes.AsSpan(0, length));
    }

    /// <summary>
    /// Covers every value both sides share, in fixed order under the "ask" word, so changing any of
    /// them changes ts.
    /// </summary>
    public static byte[] Ts(byte[] cs, byte[] deviceKey, byte[] commit,
        byte[] hubKey, byte[] value, byte[] offerHash) =>
        SHA256.HashData(Join("ask", cs, deviceKey, commit, hubKey, value, offerHash));

    public static byte[]? LinkKey(byte[] ts, byte[] devicePrivate,
        byte[] deviceKey, byte[] hubKey)
    {
        var shared = SharedLinkWire.Shared(devicePrivate, hubKey);
        if (shared is null) return null;
        try
        {
            // ts fills the first two arguments; a null shared secret has already returned null,
            // and the secret is zeroed even if this throws.
            return SharedLinkWire.LinkKey(ts, ts, shared, deviceKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(shared);
        }
    }

    public static SharedLinkCodeRead? Read(byte[] data, bool own,
        byte[] codeKey, byte[] deviceKey, byte[] commit)
    {
        // Data not marked own is never opened and reads as null, as does data that fails to open
        // under the code key.
        var bytes = own ? SharedLinkWire.OpenBytes(codeKey, data) : null;
        if (bytes is null) return null;
        try
        {
            var message = SharedLinkMessage.Parse(bytes);
            if (message is null) return null;
            // An offer is parsed against the device key and commit; a full notice counts only when
            // its to field equals B64u of the device key, and an unknown t or why reads as null.
            return message.Text("t") switch
            {
                "offer" => SharedLinkOffer.Parse(bytes, deviceKey, commit) is { } offer ?
                    new SharedLinkCodeRead.Offered(offer) : null,
                "full" when message.Text("to") == SharedLinkWire.B64u(deviceKey) =>
                    message.Text("why") switch
                    {
                        "busy" => new SharedLinkCodeRead.Full(true),
                        "ended" => new SharedLinkCodeRead.Full(false),
                        _ => null
                    },
                _ => null
            };
        }
        finally
        {
            // The opened plaintext is zeroed on every path, including parse failures and
            // exceptions.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Concatenates the Label bytes, the ASCII word, then each part, with no lengths or separators
    /// between them.
    /// </summary>
    private static byte[] Join(string word, params byte[][] after)
    {
        var bytes = new List<byte>(SharedLinkJoinDigits.Label.ToArray());
        bytes.AddRange(Encoding.ASCII.GetBytes(word));
        foreach (var part in after) bytes.AddRange(part);
        return bytes.ToArray();
    }
}
