using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Valberix.Owner.Reads;

/// What the owner reads of a join code: enough to show "intake-guest
/// (dedicated), signing in as runtask", never the secret.
public sealed record JoinCode(bool Ok, string RequestId, string Name, string Kind, double ExpiresAt,
    string? Code = null, string? Line = null)
{
    /// <summary>
    /// A record's generated ToString would print Code and Line, so this override keeps them out of
    /// logs.
    /// </summary>
    public override string ToString() => $"JoinCode {{ Name = {Name}, Kind = {Kind}, code not shown }}";
}

/// Asks the server to register a join code — :api/auth/add-join.
public sealed record JoinAsk(string Kind);

/// The portable agent fields, shared by both hatch paths — agent/runtime/
/// role/reports-to is the same record whether it lands on one surface or
/// all of an account's.
public sealed record AgentAsk(string BaseSha256, string Agent, string Runtime, string Role, string? ReportsTo);

/// Asks runner=base to hatch on the asker's own surface.
public sealed record AccountAgentAsk(string BaseSha256, string Agent, string Account,
    string Role, string? ReportsTo = null);

/// What the server won back from the operator surface: the hatched
/// postflight, held until imprinted.
public sealed record ServerAgentReceipt(bool Ok, string RequestId, string? Agent, string? Server,
    string? Runtime, long Job, string? Revision, string? Sha256);

public static partial class ServerNames
{
    /// <summary>
    /// Starts with a lowercase letter, 2 to 31 characters in all. \z also rejects a trailing
    /// newline.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\A[a-z][a-z0-9-]{1,30}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex ServerName();

    /// <summary>
    /// 1 to 64 characters.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex MachineName();

    /// <summary>
    /// For example "AB12-CD34": uppercase only, with 4 to 6 characters after the dash.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\A[A-Z0-9]{4}-[A-Z0-9]{4,6}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    internal static partial System.Text.RegularExpressions.Regex DeviceCode();

    public static bool IsServer(string name) => ServerName().IsMatch(name);
    public static bool IsMachine(string name) => MachineName().IsMatch(name);
}

/// This checks a sign-in link before a browser is opened on this machine,
/// and a device flow is the one place the sign-in origin comes from something
/// our own TLS did not vouch for — a compromised relay can answer a
/// perfectly ordinary poll with somewhere else to go. So the origin is
/// pinned before the user is sent anywhere: https, no userinfo, no
/// explicit port, a host from the given list. Anything else returns null
/// and the caller says where we were invited to go.
public static class SignInLinks
{
    public static System.Uri? Of(string text, IReadOnlyCollection<string> hosts)
    {
        if (!System.Uri.TryCreate(text, System.UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != System.Uri.UriSchemeHttps || uri.UserInfo.Length > 0 || !uri.IsDefaultPort) return null;
        // The port is taken from the string, not from Uri.Port — which is
        // already normalised to the default by the time it is read.
        var rest = text[(text.IndexOf("://", System.StringComparison.Ordinal) + 3)..];
        var stop = rest.IndexOfAny(['/', '?', '#']);
        // Userinfo is already rejected, so a colon before the first '/', '?' or '#' means a port,
        // even ":443", or an IPv6 literal; both are refused.
        if (((stop < 0) ? rest : rest[..stop]).Contains(':')) return null;
        // Hosts are compared lowercased, so list entries must be lowercase unless the collection
        // compares case-insensitively.
        return hosts.Contains(uri.Host.ToLowerInvariant()) ? uri : null;
    }
}

/// The same reader as scripts/kit.js, so the receipt card the owner sees
/// reads exactly as the CLI's did.

internal static class Lenient
{
    /// <summary>
    /// Numbers, booleans and JSON null all give null; nothing is converted.
    /// </summary>
    public static string? Text(JsonElement? value) =>
        value is { ValueKind: JsonValueKind.String } e
            ? e.GetString()
            : null;

    public static IReadOnlyList<string>? Strings(JsonElement? value)
    {
        if (value is not { ValueKind: JsonValueKind.Array } array) return null;
        var list = new List<string>();
        foreach (var e in array.EnumerateArray())
        {
            // One non-string element makes the whole result null, never a partial list. An empty
            // array gives an empty list.
            if (e.ValueKind != JsonValueKind.String) return null;
            list.Add(e.GetString()!);
        }
        return list;
    }

    public static IReadOnlyDictionary<string, string>? Texts(JsonElement? value)
    {
        if (value is not { ValueKind: JsonValueKind.Object } o) return null;
        var dict = new Dictionary<string, string>(System.StringComparer.Ordinal);
        foreach (var property in o.EnumerateObject())
        {
            // Any non-string value nulls the whole map. A repeated key keeps its last value.
            if (property.Value.ValueKind != JsonValueKind.String) return null;
            dict[property.Name] = property.Value.GetString()!;
        }
        return dict;
    }
}
