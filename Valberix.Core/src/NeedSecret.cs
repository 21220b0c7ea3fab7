using System.Text.Json;

namespace Valberix.Core;

/// <summary>A remembered need for a secret. Kind is "api_key" or "login";
/// Env is the named key; Site is the full login page; Give carries a
/// secret's variables. Saved is the stored secret reference, and
/// Clarified is true once a clarified value was stored.</summary>
public sealed record NeedSecret(string Kind, string? Env, string? Site,
        IReadOnlyDictionary<string, string> Give, string? Saved,
        bool Clarified = false)
{
    /// <summary>Parses one stored JSON object, trusting nothing:
    /// an unknown kind falls back to api_key, env must be a clean
    /// name, site must be an absolute address (https/http only),
    /// give must be an object of strings and keeps only the values
    /// "use" or "read", saved must be a secret reference.
    /// Returns null only when the shape is unusable.</summary>
    public static NeedSecret? From(JsonElement? raw)
    {
        // Null or non-object input is the only case that yields null.
        if (raw is not { ValueKind: JsonValueKind.Object } r) return null;
        // Anything other than the exact string "login", including absence or a non-string, becomes
        // api_key.
        string kind = Str(r, "kind") == "login" ? "login" : "api_key";
        string? env = Str(r, "env");
        if (env is not null && !Patterns.Variable().IsMatch(env)) env = null;
        string? site = Str(r, "site");
        if (site is not null && !IsAddress(site)) site = null;
        var give = new Dictionary<string, string>();
        // One non-string value discards the whole give map. String values other than use or read
        // are dropped one by one.
        if (r.TryGetProperty("give", out JsonElement g)
         && g.ValueKind is JsonValueKind.Object
         && g.EnumerateObject().All(p => p.Value.ValueKind is JsonValueKind.String))
            foreach (JsonProperty p in g.EnumerateObject()) if (p.Value.GetString() is "use" or "read") give[p.Name] = p.Value.GetString()!;
        string? saved = Str(r, "saved");
        if (saved is not null && !Patterns.SecretReference().IsMatch(saved)) saved = null;
        // Any present non-null value sets this, whatever its type.
        bool clarified = r.TryGetProperty("clarified", out JsonElement c)
            && c.ValueKind is not JsonValueKind.Null;
        return new NeedSecret(kind, env, site, give, saved, clarified);
    }

    static bool IsAddress(string text) =>
        Uri.TryCreate(text, UriKind.Absolute, out Uri? u)
        && u.Scheme is "https" or "http" && u.Host.Length > 0 && u.UserInfo.Length == 0;

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind is JsonValueKind.String ? v.GetString() : null;
}

public sealed record MobileEnrollment(string Device, string Label, string Key, double? Since = null);
/// <summary>A non-secret enrolled-device metadata row. Never contains private key material.</summary>
public sealed record EnrolledDevice(string DeviceId, string Name, string PublicKey);
public sealed record MobileDeviceList(string Db, IReadOnlyList<MobileDevice> Devices)
{
    /// <summary>
    /// Only an explicit true counts. This is null when no device is flagged, and the first one when
    /// several are.
    /// </summary>
    public MobileDevice? ThisDevice => Devices.FirstOrDefault(d => d.ThisDevice == true);
}
public sealed record MobileDevice(string Device, string Label, string? Address,
        bool? Key = null, double? Since = null, double? LastSeen = null,
        bool? ThisDevice = null, string? Kind = null);
