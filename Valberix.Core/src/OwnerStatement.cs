using System.Security.Cryptography;
using System.Text;

namespace Valberix.Core;

// The owner-signed statements, built in the one canonical spelling
// (CanonicalJson: sorted keys, no gap after a colon or a comma). They are
// signed and verified as these exact texts, so each kind of statement has one
// true form here. At - the time, in seconds - is passed in; Now gives the
// clock's.
public static class OwnerStatement
{
    /// <summary>A statement, as the one version, the network's name, and at,
    /// with the given fields, in the one canonical spelling.</summary>
    private static string Make(string kind, string fleet, long at, params (string Key, object? Value)[] fields)
    {
        // v is a long so it writes as "1". A double 1.0 would write "1.0" and change every signed
        // text.
        var statement = new Dictionary<string, object?>
        {
            ["v"] = 1L, ["kind"] = kind, ["fleet"] = fleet, ["at"] = at,
        };
        // A field named v, kind, fleet or at replaces the base value rather than being refused.
        // Insertion order does not matter, since Write sorts the keys.
        foreach (var (key, value) in fields) statement[key] = value;
        // The dictionary goes in as a sequence of pairs, so keys come out in code-point order. A
        // pin, for example, comes out as at, fleet, kind, machine, recipient, v.
        return CanonicalJson.Write(statement);
    }

    /// <summary>A statement pinning a machine to a recipient.</summary>
    public static string Pin(string fleet, string machine, string recipient, long at) =>
        Make("pin", fleet, at, ("machine", machine), ("recipient", recipient));

    /// <summary>A statement unpinning a machine.</summary>
    public static string Unpin(string fleet, string machine, long at) =>
        Make("unpin", fleet, at, ("machine", machine));

    /// <summary>A statement binding recovery to a new recipient.</summary>
    public static string Recovery(string fleet, string recipient, long at) =>
        Make("recovery", fleet, at, ("recipient", recipient));

    /// <summary>A statement granting a login (by email) the right to use an agent
    /// on a machine.</summary>
    public static string Grant(string fleet, string login, string agent, string machine, long at) =>
        Make("grant", fleet, at, ("login", login.ToLowerInvariant()), ("agent", agent), ("machine", machine));

    /// <summary>A statement granting a login (by email) the right to use a model
    /// site on the machine running that agent.</summary>
    public static string ModelGrant(string fleet, string login, string agent, string machine, string site, long at) =>
        Make("model_grant", fleet, at, ("login", login.ToLowerInvariant()), ("agent", agent), ("machine", machine), ("site", site));

    /// <summary>A statement taking such a grant off a login.</summary>
    public static string Ungrant(string fleet, string login, string agent, long at) =>
        Make("ungrant", fleet, at, ("login", login.ToLowerInvariant()), ("agent", agent));

    /// <summary>A statement putting a login in the network's pool.</summary>
    public static string Pool(string fleet, string login, long at) =>
        Make("pool", fleet, at, ("login", login.ToLowerInvariant()));

    /// <summary>A statement taking a login out of the pool.</summary>
    public static string Unpool(string fleet, string login, long at) =>
        Make("unpool", fleet, at, ("login", login.ToLowerInvariant()));

    /// <summary>A statement making one pooled login the default.</summary>
    public static string DefaultPool(string fleet, string login, long at) =>
        Make("default_pool", fleet, at, ("login", login.ToLowerInvariant()));

    /// <summary>A statement replacing a login's sealed copy, named by its SHA-256.</summary>
    public static string Replace(string fleet, string login, string sha256, long at) =>
        Make("replace", fleet, at, ("login", login.ToLowerInvariant()), ("sha256", sha256));

    /// <summary>The checksum of a sealed copy: the SHA-256 of its UTF-8 text, as
    /// lower-case hex.</summary>
    public static string Checksum(string sealedCopy) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sealedCopy)));

    /// <summary>A statement setting how many hosts are needed, and the one called.</summary>
    public static string DoorCall(string fleet, long need, string call, long at) =>
        Make("door-call", fleet, at, ("need", need), ("call", call));

    /// <summary>A statement setting one host's mode.</summary>
    public static string DoorMode(string fleet, string host, string mode, long at) =>
        Make("door-mode", fleet, at, ("host", host), ("mode", mode));

    /// <summary>A statement naming one key of a device.</summary>
    public static string OwnerDevice(string fleet, string device, string key, long at) =>
        Make("owner-device", fleet, at, ("device", device), ("key", key));

    /// <summary>
    /// This gives whole seconds since the Unix epoch in UTC, as a long, so at is always written as
    /// a whole number.
    /// </summary>
    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
